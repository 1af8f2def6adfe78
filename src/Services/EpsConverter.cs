using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MultiTables.Services;

/// <summary>
/// Конвертер PostScript/EPS → SVG.
/// На вход поступает текстовое содержимое EPS. На выходе — строка SVG.
/// </summary>
public static class EpsConverter
{
    /// <summary>Прочитать EPS из файла и вернуть SVG.</summary>
    public static string FromFile(string epsPath, string background = "white", string foreground = "black")
    {
        string content = System.IO.File.ReadAllText(epsPath);
        return FromString(content, background, foreground);
    }

    /// <summary>Конвертировать строку с содержимым EPS в SVG.</summary>
    public static string FromString(string epsText, string background = "white", string foreground = "black")
    {
        // Простейший разбор: ищем команды rectfill (rf) с параметрами
        // Формат: X Y W H rf
        // Шаблон: четыре числа, затем rf
        var rfPattern = new Regex(@"(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+rf",
            RegexOptions.Compiled);

        var rects = new System.Collections.Generic.List<(float x, float y, float w, float h)>();

        foreach (Match m in rfPattern.Matches(epsText))
        {
            float x = P(m, 1), y = P(m, 2), w = P(m, 3), h = P(m, 4);
            // A negative size runs back from the corner, as rectfill fills it.
            rects.Add((Math.Min(x, x + w), Math.Min(y, y + h), Math.Abs(w), Math.Abs(h)));
        }

        if (rects.Count == 0)
            throw new FormatException("Нет команд rf в EPS.");

        // Считаем габаритную рамку
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (var (x, y, w, h) in rects)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x + w);
            maxY = Math.Max(maxY, y + h);
        }

        float outerX = minX - 1;    // с отступом 1 уровня сетки
        float outerY = minY - 1;
        float outerW = maxX - minX + 2;
        float outerH = maxY - minY + 2;

        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{F(outerX)} {F(outerY)} {F(outerW)} {F(outerH)}\" width=\"{F(outerW)}\" height=\"{F(outerH)}\">");

        if (background != "none")
            sb.AppendLine($"  <rect x=\"{F(outerX)}\" y=\"{F(outerY)}\" width=\"{F(outerW)}\" height=\"{F(outerH)}\" fill=\"{background}\"/>");

        // scale(1,-1) типичен для PDF/Postscript → SVG mapping
        float tx = -(outerY * 2 + outerH);
        sb.AppendLine($"  <g fill=\"{foreground}\" transform=\"scale(1,-1) translate(0,{F(tx)})\">");

        foreach (var (x, y, w, h) in rects)
            sb.AppendLine($"    <rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\"/>");

        sb.AppendLine("  </g>");
        sb.Append("</svg>");

        return sb.ToString();
    }

    private static float P(Match m, int g) =>
        float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);

    private static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
