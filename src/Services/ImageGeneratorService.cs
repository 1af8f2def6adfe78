/*
 * Turns a list of label columns into one white bitmap with an outer border, drawing each cell's
 * text or image inside a table layout. GenerateImage sizes the canvas from the printing
 * StackElements and places them side by side, or stacked when the first is vertical. It calls
 * RenderStackElement for each one; that method splits the space into rows by HeightRatio and each
 * row into sections by WidthRatio, then hands each section to DrawImage or DrawText. Both drawing
 * methods use PushRotation to turn content about the section centre. Parsed SVGs live in a static
 * cache keyed by SVG text and shared by all instances until ClearSvgCache, while typefaces are
 * cached per instance by family, italic and bold.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using MultiTables.Models;
using Svg;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Text;

namespace MultiTables.Services;
public class ImageGeneratorService : IImageGeneratorService
{
    /// <summary>
    /// Масштаб рендера.
    /// </summary>
    public const double RenderScale = 13.0;

    /// <summary>
    /// The key uses the family name and two flags, so sections with the same key share one Typeface
    /// for the life of this service instance.
    /// </summary>
    private readonly ConcurrentDictionary<(string Family, bool Italic, bool Bold), Typeface> _typefaceCache = new();
    // Кэш загруженных SVG по содержимому (чтобы не парсить одну и ту же иконку каждый рендер)
    private static readonly ConcurrentDictionary<string, Svg.Skia.SKSvg> SvgCache = new();

    // ─── Общие настройки рендера, создаются 1 раз ────────────────────
    public static readonly RenderOptions SharedRenderOptions = new()
    {
        BitmapInterpolationMode = BitmapInterpolationMode.None,
        TextRenderingMode = Avalonia.Media.TextRenderingMode.SubpixelAntialias,
        EdgeMode = EdgeMode.Antialias,
    };

    /// <summary>
    /// Disposes every cached SKSvg and empties the cache, so the next request for any SVG text
    /// parses it again.
    /// </summary>
    public static void ClearSvgCache()
    {
        foreach (var svg in SvgCache.Values) svg.Dispose();
        SvgCache.Clear();
    }
    /// <summary>
    /// The full SVG text is the key, so identical icons reuse one parse, while any difference in
    /// the text, even whitespace, creates a new entry.
    /// </summary>
    private static SkiaSharp.SKPicture? GetOrLoadSvgPicture(string svgContent)
    {
        return SvgCache.GetOrAdd(svgContent, content =>
        {
            var svg = new Svg.Skia.SKSvg();
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            svg.Load(stream);
            return svg;
        })?.Picture;
    }

    /// <summary>
    /// Returns null for an empty list or when no element is printing. Direction, border visibility,
    /// radius and thickness all come from the first element of the full list, even when that
    /// element is not printing. scale is pixels per logical unit, and zero or negative falls back
    /// to 8.
    /// </summary>
    public Bitmap? GenerateImage(IReadOnlyList<StackElements> stackElements, double scale = 8)
    {
        if (stackElements.Count == 0) return null;
        if (scale <= 0) scale = 8;

        bool isVertical = stackElements[0].IsVertical;

        var vis = stackElements.Where(e => e.IsPrinting).ToList();
        if (vis.Count == 0) return null;

        // Horizontally, columns sit left to right, so the width is the sum of widths and the
        // height is the tallest one. Vertically, each element's Width runs along Y and its Height
        // along X. For example, widths 10 and 12 with heights 30 and 28 give 22 by 30
        // horizontally, or 30 by 22 vertically.
        double totalWidth  = isVertical ? vis.Max(e => e.Height) : vis.Sum(e => e.Width);
        double totalHeight = isVertical ? vis.Sum(e => e.Width)  : vis.Max(e => e.Height);
        // The 1.0 floor keeps the canvas at least one logical unit on each side when all sizes are
        // zero.
        totalWidth  = Math.Max(totalWidth,  1.0);
        totalHeight = Math.Max(totalHeight, 1.0);

        // Ceiling rounds up so the last element is not clipped: 22.3 units at scale 8 gives 178.4,
        // stored as 179 pixels.
        int pixelWidth  = (int)Math.Max(Math.Ceiling(totalWidth  * scale), 1);
        int pixelHeight = (int)Math.Max(Math.Ceiling(totalHeight * scale), 1);

        // At 96 DPI one device-independent unit equals one pixel, so all later drawing works
        // directly in pixel coordinates.
        var bmp = new RenderTargetBitmap(new PixelSize(pixelWidth, pixelHeight), new Vector(96, 96));

        // The context is disposed when the method returns, after the outer border is drawn, which
        // finishes the drawing into bmp.
        using var ctx = bmp.CreateDrawingContext(true);

        // ─── ОДИН раз включаем опции и заливаем фон ─────────────────────────
        ctx.PushRenderOptions(SharedRenderOptions);
        ctx.FillRectangle(Brushes.White, new Rect(0, 0, pixelWidth, pixelHeight));

        double currentOffset = 0;
        int lastIndex = vis.Count - 1;

        // An exception in one element skips the rest, but the bitmap is still returned with its
        // outer border drawn.
        try
        {
            for (int index = 0; index <= lastIndex; index++)
            {
                var element = vis[index];
                // drawBorder is false for the last element because no neighbour follows it, and
                // the outer border covers that edge.
                bool isLast = index == lastIndex;

                if (isVertical)
                {
                    // The last element takes whatever length remains rather than its own Width, so
                    // the run ends exactly at the canvas edge.
                    double elemWidth = isLast ? totalHeight - currentOffset : element.Width;
                    // Vertically, each element spans the full canvas width and moves down by its
                    // Width; the separator to the next element is drawn along its bottom.
                    RenderStackElement(ctx, element, 0, currentOffset, totalWidth, elemWidth, scale, drawBorder: !isLast,
                                       isVertical: true, stackElements[0].BorderThick);
                    currentOffset += elemWidth;
                }
                else
                {
                    double elemWidth = isLast ? totalWidth - currentOffset : element.Width;
                    RenderStackElement(ctx, element, currentOffset, 0, elemWidth, totalHeight, scale, drawBorder: !isLast,
                                       isVertical: false, stackElements[0].BorderThick);
                    currentOffset += elemWidth;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }

        // The outer border follows the first element's IsShowBorder. A hidden border is still
        // painted, in white, over the same edge pixels.
        var brush = stackElements[0].IsShowBorder ? Brushes.Black : Brushes.White;

        DrawOuterBorders(ctx, pixelWidth, pixelHeight, brush, stackElements[0].BorderRadius, stackElements[0].BorderThick);

        return bmp;
    }

    /// <summary>
    /// Draws one element as a table. Offsets and sizes arrive in logical units and are multiplied
    /// by scale; thickness is already in pixels. Separator bars sit inside each cell along its
    /// right and bottom edges.
    /// </summary>
    private void RenderStackElement(DrawingContext ctx,
                                    StackElements listElements,
                                    double offsetX, double offsetY,
                                    double width, double height,
                                    double scale,
                                    bool drawBorder,
                                    bool isVertical,
                                    double thickness = 6)
    {
        int rowCount = listElements.ElementsList.Count;
        if (rowCount == 0) return;

        var brushColor    = listElements.IsShowBorder ? Brushes.Black : Brushes.White;
        // drawBorder marks a boundary with the next element: the right edge of each row's last
        // section in horizontal layout, and the bottom of the last row in vertical layout.
        bool drawVertical = drawBorder && !isVertical;
        bool drawHorizontal = drawBorder && isVertical;

        // Ratios are relative: rows of 1, 1 and 2 in a height of 40 get 10, 10 and the remaining
        // 20.
        double totalRatio = listElements.ElementsList.Sum(e => e.HeightRatio);
        double currentY = offsetY;

        for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            var row = listElements.ElementsList[rowIndex];

            // The last row runs to offsetY + height, so rounding in the ratio shares leaves no gap
            // at the bottom.
            double rowHeight = (rowIndex == rowCount - 1)
                ? (offsetY + height - currentY)
                : (height * row.HeightRatio / totalRatio);

            double pixelRowHeight = rowHeight * scale;
            double pixelY = currentY * scale;

            // Every row except the last gets a bottom bar; the last row gets one only when another
            // element follows below.
            bool bottomBorder = (rowIndex < rowCount - 1) || drawHorizontal;

            int sectionCount = row.Sections.Count;
            double totalSectionRatio = row.Sections.Sum(s => s.WidthRatio);
            double currentX = offsetX;

            for (int sectionIndex = 0; sectionIndex < sectionCount; sectionIndex++)
            {
                var section = row.Sections[sectionIndex];

                // With WidthRatio 1 and 3 in width 20 at offsetX 5, the first section is 5 wide
                // and the last runs from 10 to 25, so it is 15 wide.
                double sectionWidthLogical = (sectionIndex == sectionCount - 1)
                    ? (offsetX + width - currentX)
                    : (width * section.WidthRatio / totalSectionRatio);

                double pixelSectionWidth = sectionWidthLogical * scale;
                double pixelX = currentX * scale;

                // Белый фон секции
                ctx.FillRectangle(Brushes.White, new Rect(pixelX, pixelY, pixelSectionWidth, pixelRowHeight));

                // Images take priority: a section with a bitmap or the SVG flag is never drawn as
                // text, even when it has Text.
                if (section.ImageBitmap != null || section.IsSvg)
                    DrawImage(ctx, section, pixelX, pixelY, pixelSectionWidth, pixelRowHeight);
                else if (section.Text is not null)
                    DrawText(ctx, section, pixelX, pixelY, pixelSectionWidth, pixelRowHeight, scale);

                // Разделитель между секциями
                if (sectionIndex < sectionCount - 1 || drawVertical)
                    ctx.FillRectangle(brushColor,
                        new Rect(pixelX + pixelSectionWidth - thickness, pixelY, thickness, pixelRowHeight));
                // Bars are drawn after the content, so they overlap its edge rather than being
                // hidden under it.
                if (bottomBorder)
                    ctx.FillRectangle(brushColor,
                        new Rect(pixelX, pixelY + pixelRowHeight - thickness, pixelSectionWidth, thickness));

                currentX += sectionWidthLogical;
            }

            currentY += rowHeight;
        }
    }

    /// <summary>
    /// Returns a disposable that undoes the rotation, and callers wrap a single draw in using so
    /// the transform is popped right after it. A zero angle pushes nothing and returns
    /// Disposable.Empty. The angle is in degrees, about the centre of the section rectangle.
    /// </summary>
    private IDisposable PushRotation(DrawingContext ctx, Section section,
        double sectionX, double elementY,
        double sectionWidth, double elementHeight)
    {
        if (section.RotateAngle == 0) return Disposable.Empty;

        double centerX = sectionX + sectionWidth / 2;
        double centerY = elementY + elementHeight / 2;

        // Матрица: перенести в (0,0) → повернуть → вернуть обратно
        var matrix = Matrix.CreateTranslation(-centerX, -centerY)
                   * Matrix.CreateRotation(section.RotateAngle * Math.PI / 180.0)
                   * Matrix.CreateTranslation(centerX, centerY);

        // Возвращает инструмент для состояния в графическом контексте для
        // сложных фигур 
        return ctx.PushTransform(matrix);
    }
    /// <summary>
    /// Fits the image inside the section minus padding while keeping its aspect ratio. It then
    /// places the image by the section's horizontal text alignment and vertical alignment, and
    /// draws it under the section's rotation.
    /// </summary>
    private void DrawImage(DrawingContext ctx, Section section,
        double sectionX, double elementY,
        double sectionWidth, double elementHeight)
    {
        var padding = section.ImagePadding;
        bool isSvg = section.IsSvg;
        string? svgContent = section.SvgContent;
        var raster = section.ImageBitmap;
        var textAlign = section.HorizontalTextAlignment;
        var vertAlign = section.VerticalAlign;

        // Padding is multiplied by 3 to get pixels, so Left 2 and Right 2 remove 12 pixels of
        // width. If padding uses up the whole area, nothing is drawn.
        double availableX = sectionX + padding.Left * 3;
        double availableY = elementY + padding.Top * 3;
        double availableWidth = sectionWidth - (padding.Left + padding.Right) * 3;
        double availableHeight = elementHeight - (padding.Top + padding.Bottom) * 3;

        if (availableWidth <= 0 || availableHeight <= 0) return;

        // Аспект доступной области
        double areaAspect = availableWidth / availableHeight;
        double imageAspect;

        if (isSvg)
        {
            if (svgContent == null) return;
            // The natural size is the picture's cull rectangle, and only its ratio is used here.
            var svgSize = GetSvgNaturalSize(svgContent);
            imageAspect = svgSize.Width / svgSize.Height;
        }
        else
        {
            if (raster == null) return;
            var rasterSize = raster.PixelSize;
            imageAspect = (double)rasterSize.Width / rasterSize.Height;
        }

        // Fit → contain: масштабируем чтобы влезло целиком, сохраняя пропорции
        double drawW, drawH;
        // For example, a 200 by 100 area (aspect 2) with an image of aspect 4 is width-bound and
        // gives 200 by 50; an image of aspect 1 is height-bound and gives 100 by 100.
        if (imageAspect > areaAspect)
        {
            drawW = availableWidth;
            drawH = availableWidth / imageAspect;
        }
        else
        {
            drawH = availableHeight;
            drawW = availableHeight * imageAspect;
        }

        // Горизонтальное выравнивание
        double posX = textAlign switch
        {
            Avalonia.Media.TextAlignment.Left => availableX,
            Avalonia.Media.TextAlignment.Right => availableX + availableWidth - drawW,
            _ => availableX + (availableWidth - drawW) / 2,
        };

        // Вертикальное выравнивание
        double posY = vertAlign switch
        {
            Avalonia.Layout.VerticalAlignment.Top => availableY,
            Avalonia.Layout.VerticalAlignment.Bottom => availableY + availableHeight - drawH,
            _ => availableY + (availableHeight - drawH) / 2,
        };

        if (isSvg)
        {
            if (svgContent == null) return;
            // The SVG is rasterised at the fitted size truncated to whole pixels, so it stays
            // sharp instead of being scaled as a bitmap. A size under one pixel yields null and
            // draws nothing.
            using var svgBmp = RenderSvgToBitmap(svgContent, (int)drawW, (int)drawH);
            if (svgBmp == null) return;

            // rot is declared after svgBmp, so it is disposed first at the end of the block,
            // popping the transform before the bitmap is released.
            using var rot = PushRotation(ctx, section, sectionX, elementY, sectionWidth, elementHeight);
            ctx.DrawImage(svgBmp,
                new Rect(0, 0, svgBmp.PixelSize.Width, svgBmp.PixelSize.Height),
                new Rect(posX, posY, drawW, drawH));
        }
        else
        {
            if (raster == null) return;
            // Растровая картинка — DrawImage с дестинейшн-rect
            // (least-destructive для rotate: используем одинаковый push/pop)
            using var rot = PushRotation(ctx, section, sectionX, elementY, sectionWidth, elementHeight);
            // The source rect is the whole raster in pixels, and the destination rect scales it to
            // the fitted size and position.
            ctx.DrawImage(raster,
                new Rect(0, 0, raster.PixelSize.Width, raster.PixelSize.Height),
                new Rect(posX, posY, drawW, drawH));
        }
    }

    /// <summary>
    /// Lays out RenderedText with wrapping and alignment, then positions it by the vertical
    /// alignment. For angles that are not a multiple of 180, the layout is built for the turned
    /// section, so the wrapping width is the section height.
    /// </summary>
    private void DrawText(DrawingContext ctx, Section section,
        double sectionX, double elementY,
        double sectionWidth, double elementHeight,
        double scale)
    {
        string? text = section.RenderedText;
        if (text == null) return;

        // FontSize divided by 4.5 gives logical units, and multiplying by scale gives pixels:
        // FontSize 18 at scale 8 becomes 4 units, or 32 pixels.
        double baseFontSize = section.FontSize / StackElements.VisualScale;
        double fontSizePx = baseFontSize * scale;

        // Only the family Name enters the key, so two families with the same Name share whichever
        // Typeface was created first.
        var key = (section.VisualFontFamily.Name, section.IsItalic, section.IsBold);
        var typeface = _typefaceCache.GetOrAdd(key, _ => new Typeface(
            section.VisualFontFamily,
            section.IsItalic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal,
            section.IsBold ? FontWeight.Bold : FontWeight.Regular
        ));

        // Angles of 90, 270 or -90 count as orthogonal, and so does any angle such as 45, since 45
        // % 180 is not 0; only multiples of 180 do not.
        bool isOrthogonal = section.RotateAngle % 180 != 0;
        double textWidthLimit = isOrthogonal ? elementHeight : sectionWidth;

        // MaxTextWidth is at least scale pixels, so a zero or tiny limit still leaves room to lay
        // out text.
        var formattedText = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSizePx,
            Brushes.Black)
        {
            TextAlignment = section.HorizontalTextAlignment,
            MaxTextWidth = Math.Max(scale, textWidthLimit)
        };

        // ЦЕНТР РОТАЦИИ
        double centerX = sectionX + sectionWidth / 2;
        double centerY = elementY + elementHeight / 2;

        double left, right, pointY;

        if (isOrthogonal)
        {
            // Ровно крутили, значит рассчитываем позицию относительно пограничных Y
            switch (section.VerticalAlign)
            {
                // Under a quarter turn, the layout's vertical axis lies across the section's
                // width, so Top and Bottom are measured from centerY by half the section width.
                case Avalonia.Layout.VerticalAlignment.Top:
                    left = centerY - (sectionWidth / 2);
                    right = left + formattedText.Height;
                    break;
                case Avalonia.Layout.VerticalAlignment.Bottom:
                    right = centerY + (sectionWidth / 2);
                    left = right - formattedText.Height;
                    break;
                default: // Center
                    left = centerY - formattedText.Height / 2;
                    right = left + formattedText.Height;
                    break;
            }
            pointY = left;
        }
        else
        {
            // Здесь вертикальное выравнивание зависит от конкретных выставленных координат для не-вращения
            switch (section.VerticalAlign)
            {
                // Top puts the text's top at the section top, Bottom ends it at the section
                // bottom, and Center puts its middle on centerY.
                case Avalonia.Layout.VerticalAlignment.Top:
                    left = elementY;
                    right = left + formattedText.Height;
                    break;
                case Avalonia.Layout.VerticalAlignment.Bottom:
                    right = elementY + elementHeight;
                    left = right - formattedText.Height;
                    break;
                default: // Center
                    left = centerY - formattedText.Height / 2;
                    right = left + formattedText.Height;
                    break;
            }
            pointY = left;
        }

        // Rotated text starts half the section height left of centre, so its box, as wide as the
        // section is tall, is centred on centerX before turning. Unrotated text starts at the
        // section's left edge and aligns within MaxTextWidth.
        var textPoint = isOrthogonal
            ? new Point(centerX - elementHeight / 2, pointY)
            : new Point(sectionX, pointY);

        // The rotation applies only to this DrawText call and is popped when the using block ends.
        using (var rot = PushRotation(ctx, section, sectionX, elementY, sectionWidth, elementHeight))
            ctx.DrawText(formattedText, textPoint);
    }

    /// <summary>
    /// Strokes the canvas outline in pixels. A pen is centred on its path, so the rectangle is
    /// inset by half the thickness: thickness 6 on 200 by 100 gives a rect at (3,3) sized 194 by
    /// 94. The corner radius is borderRadius times 4, and the transparent fill leaves the content
    /// visible.
    /// </summary>
    private void DrawOuterBorders(DrawingContext ctx,
                           double scaledWidth, double scaledHeight,
                           IImmutableSolidColorBrush brushColor,
                                int borderRadius = 0,
                                double thickness = 6)
    {
        var borderPen = new ImmutablePen(brushColor, thickness);
        var inset     = thickness / 2;   // компенсация clip в RenderTargetBitmap
        var borderRect = new Rect(inset, inset,
                                scaledWidth  - thickness,
                                scaledHeight - thickness);
        ctx.DrawRectangle(Brushes.Transparent, borderPen, borderRect, borderRadius * 4, borderRadius * 4);
    }

    /// <summary>
    /// Returns SKSize.Empty when no picture was produced or its cull rect is empty.
    /// </summary>
    private static SkiaSharp.SKSize GetSvgNaturalSize(string svgContent)
    {
        var picture = GetOrLoadSvgPicture(svgContent);
        if (picture is null) return SkiaSharp.SKSize.Empty;
        var cull = picture.CullRect;
        return cull.IsEmpty ? SkiaSharp.SKSize.Empty : new SkiaSharp.SKSize(cull.Width, cull.Height);
    }

    /// <summary>
    /// Рендерит SVG-picture в новый Bitmap нужных размеров.
    /// Буфер очищается в Transparent.
    /// </summary>
    private static Bitmap? RenderSvgToBitmap(string svgContent, int width, int height)
    {
        // A zero or negative size leaves nothing to render and returns null.
        if (width <= 0 || height <= 0) return null;

        var picture = GetOrLoadSvgPicture(svgContent);
        if (picture is null) return null;

        var cull = picture.CullRect;
        if (cull.IsEmpty) return null;

        // Рендерим SVG на SKBitmap
        using var skBitmap = new SkiaSharp.SKBitmap(width, height, false);
        using var canvas   = new SkiaSharp.SKCanvas(skBitmap);

        // Clearing to transparent leaves uncovered pixels see-through, so the section's white
        // background shows through where the SVG draws nothing.
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        // Трансформация CullRect.TopLeft → (0,0), затем масштаб
        var scaleX = (float)width  / cull.Width;
        var scaleY = (float)height / cull.Height;

        // Translate comes before Scale, so the scaled top-left of the cull rect lands at the
        // origin. A cull rect at (10,20) sized 50 by 50, drawn at 100 by 100, scales by 2 and
        // shifts by (-20,-40).
        canvas.Translate(-cull.Left * scaleX, -cull.Top * scaleY);
        canvas.Scale(scaleX, scaleY);
        canvas.DrawPicture(picture);
        canvas.Flush();

        // The pixels pass to Avalonia's Bitmap as PNG, a format that keeps the transparent
        // background.
        using var skImage = SkiaSharp.SKImage.FromBitmap(skBitmap);
        using var skData = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);

        // Используем стрим напрямую, оборачивая его в Avalonia.Media.Imaging.Bitmap
        return new Bitmap(skData.AsStream());
    }
}
